// Stands in for UnityEditor.EditorPrefs: the editor's per-user settings, kept in <project>/Library/EditorPrefs.json.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.StandIn;

namespace UnityEditor
{
    public static class EditorPrefs
    {
        static readonly object s_Lock = new();
        /// <summary>
        /// Values live in a JSON file inside this project's Library folder, whereas Unity keeps
        /// EditorPrefs per user and shares them across projects.
        /// </summary>
        static string FilePath => Path.Combine(StandInPaths.ProjectPath, "Library", "EditorPrefs.json");

        static JsonObject Load() => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)).AsObject() : new JsonObject();

        static T Get<T>(string key, T defaultValue)
        {
            lock (s_Lock) return Load()[key] is JsonValue v && v.TryGetValue(out T t) ? t : defaultValue;
        }

        static void Set(string key, JsonNode value)
        {
            lock (s_Lock)
            {
                JsonObject o = Load();
                o[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value);
        public static bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public static void SetBool(string key, bool value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);

        public static bool HasKey(string key)
        {
            lock (s_Lock) return Load().ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                JsonObject o = Load();
                if (o.Remove(key)) File.WriteAllText(FilePath, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
