// Stand-in for Unity's AssetBundle read side and Resources. A bundle is a zip whose entries are asset paths holding
// the file bytes; .prefab -> GameObject (PrefabJson), images -> Texture2D, other files -> TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        static readonly HashSet<string> s_open = new HashSet<string>(StringComparer.Ordinal);
        string m_path;
        string[] m_entries;
        readonly Dictionary<string, Object> m_loaded = new Dictionary<string, Object>();

        static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                string[] entries;
                using (var zip = ZipFile.OpenRead(full)) entries = zip.Entries.Where(e => e.Name != "").Select(e => e.FullName).ToArray();
                lock (s_open)
                {
                    // Bundles are told apart by full path, so a copy under another path loads
                    // again, while Unity rejects it as a duplicate.
                    if (!s_open.Add(full))
                    {
                        Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                        return null;
                    }
                }
                return new AssetBundle { m_path = full, m_entries = entries, name = Path.GetFileName(full) };
            }
            catch (Exception)
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var op = new AssetBundleCreateRequest();
            Task.Run(() => { op.assetBundle = path == null ? null : LoadFromFile(path); op.Finish(); });
            return op;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            // The first name match is taken before the type check, so with a.png and a.prefab,
            // LoadAsset<GameObject>("a") can give null, while Unity finds the prefab.
            var entry = m_entries.FirstOrDefault(e => Matches(e, name));
            if (entry == null) return null;
            lock (m_loaded)
            {
                if (m_loaded.TryGetValue(entry, out var o) && o != null) return type.IsInstanceOfType(o) ? o : null;
                byte[] bytes;
                using (var zip = ZipFile.OpenRead(m_path))
                using (var s = zip.GetEntry(entry).Open())
                using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
                o = StandInAssets.FromBytes(entry, bytes, type);
                if (o != null) m_loaded[entry] = o;
                return type.IsInstanceOfType(o) ? o : null;
            }
        }

        public AssetBundleRequest LoadAssetAsync(string name) => LoadAssetAsync(name, typeof(Object));
        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            var op = new AssetBundleRequest();
            // The request is finished before it is returned, while in Unity it completes on a
            // later frame.
            try { op.asset = LoadAsset(name, type); } catch (Exception e) { Debug.LogException(e); }
            op.Finish();
            return op;
        }

        static bool Matches(string entry, string name)
        {
            var c = StringComparison.OrdinalIgnoreCase;
            return string.Equals(entry, name, c) || string.Equals(Path.GetFileName(entry), name, c)
                || string.Equals(Path.GetFileNameWithoutExtension(entry), name, c);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (m_loaded)
            {
                if (unloadAllLoadedObjects) foreach (var o in m_loaded.Values) DestroyImmediate(o, true);
                m_loaded.Clear();
            }
            lock (s_open) s_open.Remove(m_path);
            DestroyCore();
        }
    }

    public partial class AssetBundleManifest : Object
    {
        readonly string[] m_bundles;
        internal AssetBundleManifest(IEnumerable<string> bundles) { m_bundles = bundles.ToArray(); name = "AssetBundleManifest"; }
        internal string[] Bundles => m_bundles;
    }

    public static partial class Resources
    {
        /// <summary>
        /// The cache is keyed by file and type, so Load(path) and Load&lt;GameObject&gt;(path) give
        /// two objects, while Unity returns one.
        /// </summary>
        static readonly Dictionary<(string, Type), Object> s_cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            foreach (var file in Candidates(path))
            {
                var kind = StandInAssets.KindOf(file);
                // A file of no known kind is skipped for Object or abstract types, while Unity's
                // Load(path) returns whatever asset is there.
                if (kind != null ? !type.IsAssignableFrom(kind) : type == typeof(Object) || type.IsAbstract) continue;
                lock (s_cache)
                {
                    if (s_cache.TryGetValue((file, type), out var cached) && cached != null) return cached;
                    var o = StandInAssets.FromBytes(file, File.ReadAllBytes(file), type);
                    s_cache[(file, type)] = o;
                    return o;
                }
            }
            return null;
        }

        static IEnumerable<string> Candidates(string path)
        {
            var roots = new[] { Path.Combine(StandInPaths.PackagesRoot, "Packages"), Path.Combine(StandInPaths.ProjectPath, "Assets") };
            foreach (var root in roots.Where(Directory.Exists))
                foreach (var res in Directory.EnumerateDirectories(root, "Resources", SearchOption.AllDirectories))
                {
                    var dir = Path.GetDirectoryName(Path.Combine(res, path));
                    if (!Directory.Exists(dir)) continue;
                    foreach (var f in Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*").OrderBy(f => f, StringComparer.Ordinal))
                        if (!f.EndsWith(".meta") && Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path)) yield return f;
                }
        }

        /// <summary>
        /// Only GameObjects of GameObject.s_all and their components are returned, while Unity also
        /// returns loaded assets such as textures.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (GameObject.s_all)
                return GameObject.s_all.SelectMany(g => g.m_components.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
        }
    }

    internal static class StandInAssets
    {
        /// <summary>
        /// .uxml and .uss files load as TextAsset here, while Unity imports them as VisualTreeAsset
        /// and StyleSheet.
        /// </summary>
        static readonly string[] s_text = { ".txt", ".json", ".bytes", ".xml", ".cs", ".asmdef", ".html", ".htm", ".csv", ".yaml", ".fnt", ".md", ".uxml", ".uss" };

        internal static Type KindOf(string file)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".prefab") return typeof(GameObject);
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") return typeof(Texture2D);
            if (s_text.Contains(ext)) return typeof(TextAsset);
            return null;
        }

        // Makes the asset a file's bytes stand for; a file of no known kind becomes a blank instance of the wanted type.
        internal static Object FromBytes(string file, byte[] bytes, Type wanted)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            Object o;
            if (Path.GetFileName(file) == "AssetBundleManifest")
                o = new AssetBundleManifest(JsonSerializer.Deserialize<string[]>(Encoding.UTF8.GetString(bytes)));
            else
            {
                var kind = KindOf(file);
                if (kind == typeof(GameObject)) o = PrefabJson.Read(Encoding.UTF8.GetString(bytes));
                else if (kind == typeof(Texture2D))
                {
                    var t = new Texture2D(2, 2);
                    o = t.LoadImage(bytes) ? t : null;
                }
                else if (kind == typeof(TextAsset) || wanted == typeof(Object) || wanted.IsAbstract) o = new TextAsset(bytes);
                else o = (Object)Activator.CreateInstance(wanted, true);
            }
            if (o != null) o.name = name;
            return o;
        }
    }
}
