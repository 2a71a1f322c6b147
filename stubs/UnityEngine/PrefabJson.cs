// Stand-in for Unity's prefab files: the stand-in's own JSON form of a hierarchy (name, active, local transform,
// components with their serialized fields, children). References to objects of the same hierarchy are kept as
// {"ref": "path/from/root", "component": "type"}.
using System;
using System.Linq;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine.StandIn
{
    public static class PrefabJson
    {
        static string TypeName(Type t) => $"{t.FullName}, {t.Assembly.GetName().Name}";

        static string PathOf(Transform t, Transform root)
        {
            if (ReferenceEquals(t, root)) return "";
            if (t == null || t.parent == null) return null;
            var p = PathOf(t.parent, root);
            return p == null ? null : p == "" ? t.gameObject.name : p + "/" + t.gameObject.name;
        }

        public static string Write(GameObject root)
        {
            var rt = root.transform;
            void Ref(Utf8JsonWriter w, Object o)
            {
                var go = o as GameObject ?? (o as Component)?.gameObject;
                var path = go == null ? null : PathOf(go.transform, rt);
                if (path == null) { w.WriteNullValue(); return; }
                w.WriteStartObject();
                w.WriteString("ref", path);
                if (o is Component) w.WriteString("component", TypeName(o.GetType()));
                w.WriteEndObject();
            }
            void Vec(Utf8JsonWriter w, string name, object v) { w.WritePropertyName(name); Serialization.WriteComposite(w, v, 0, Ref); }
            void Go(Utf8JsonWriter w, GameObject go)
            {
                w.WriteStartObject();
                w.WriteString("name", go.name);
                w.WriteBoolean("active", go.activeSelf);
                var t = go.transform;
                Vec(w, "position", t.localPosition);
                Vec(w, "rotation", t.localRotation);
                Vec(w, "scale", t.localScale);
                w.WriteStartArray("components");
                foreach (var c in go.m_components.Where(c => !(c is Transform)))
                {
                    w.WriteStartObject();
                    w.WriteString("type", TypeName(c.GetType()));
                    w.WriteBoolean("enabled", c.m_enabled);
                    w.WritePropertyName("fields");
                    Serialization.WriteComposite(w, c, 0, Ref);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("children");
                foreach (var ch in t.m_children) Go(w, ch.gameObject);
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Serialization.Write(true, w => Go(w, root));
        }

        public static GameObject Read(string json, bool inScene = false)
        {
            using var doc = Serialization.Parse(json);
            int scene = inScene ? StandInScene.ActiveHandle : 0;
            var pending = new System.Collections.Generic.List<(Component, JsonElement)>();

            GameObject Go(JsonElement e)
            {
                var go = new GameObject(e.TryGetProperty("name", out var n) ? n.GetString() : "GameObject", scene);
                if (e.TryGetProperty("active", out var a)) go.m_active = a.GetBoolean();
                var t = go.transform;
                if (e.TryGetProperty("position", out var p)) t.m_pos = (Vector3)Serialization.ReadValue(p, typeof(Vector3), t.m_pos, 0, null);
                if (e.TryGetProperty("rotation", out var r)) t.m_rot = (Quaternion)Serialization.ReadValue(r, typeof(Quaternion), t.m_rot, 0, null);
                if (e.TryGetProperty("scale", out var s)) t.m_scale = (Vector3)Serialization.ReadValue(s, typeof(Vector3), t.m_scale, 0, null);
                if (e.TryGetProperty("components", out var comps))
                    foreach (var ce in comps.EnumerateArray())
                    {
                        var typeName = ce.GetProperty("type").GetString();
                        var type = FindType(typeName);
                        if (type == null || !typeof(Component).IsAssignableFrom(type))
                        {
                            // A type that is not found is left out here with a warning, where
                            // Unity keeps a missing-script component in its place.
                            Debug.LogWarning($"The referenced script ({typeName}) on this Behaviour is missing!");
                            continue;
                        }
                        var c = type == typeof(Transform) ? t : go.AddNoAwake(type);
                        if (ce.TryGetProperty("enabled", out var en)) c.m_enabled = en.GetBoolean();
                        if (ce.TryGetProperty("fields", out var f)) pending.Add((c, f));
                    }
                if (e.TryGetProperty("children", out var children))
                    foreach (var ch in children.EnumerateArray()) Go(ch).transform.SetParent(t, false);
                return go;
            }

            var root = Go(doc.RootElement);
            Object Resolve(JsonElement e, Type type)
            {
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("ref", out var rp)) return null;
                var path = rp.GetString();
                var target = path == "" ? root.transform : root.transform.Find(path);
                if (target == null) return null;
                if (e.TryGetProperty("component", out var cn))
                {
                    var ct = FindType(cn.GetString());
                    return ct == null ? null : target.GetComponent(ct);
                }
                return type == typeof(Transform) ? target : target.gameObject;
            }
            foreach (var (c, f) in pending) Serialization.ReadInto(f, c, 0, Resolve);
            if (inScene && root.activeInHierarchy) GameObject.AwakeTree(root);
            return root;
        }

        internal static Type FindType(string name)
        {
            var parts = name.Split(',', 2);
            var full = parts[0].Trim();
            var asm = parts.Length > 1 ? parts[1].Trim() : null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies().Reverse())
                if (asm == null || a.GetName().Name == asm)
                {
                    var t = a.GetType(full);
                    if (t != null) return t;
                }
            try { return Type.GetType(name); } catch { return null; }
        }
    }
}
